using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using ObvoLia.Core;
using ObvoLia.Core.Cloud;
using ObvoLia.NetBoost;
using ObvoLia.NetBoost.Boost;
using ObvoLia.NetBoost.Tunnel;

namespace ObvoLia.App.Services;

/// <summary>
/// The app's side of Net Boost: notice a running game, pick a region, register with the relay service,
/// then hand everything to the elevated helper, which starts the tunnel.
/// </summary>
public static class BoostService
{
    static string Root => Path.GetDirectoryName(Paths.Journal)!;
    public static string DevPeerPath => Path.Combine(Root, "boost", "dev-peer.cfg");

    static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvoLia", "boost.key");

    /// This PC's Boost key, created on first use and protected to this Windows account. It is a one-way
    /// lock for our own relays: they only ever learn the public half.
    public static byte[] PrivateKey()
    {
        try { if (File.Exists(KeyPath)) return ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), KeyEntropy, DataProtectionScope.CurrentUser); }
        catch { }
        var key = X25519.NewPrivateKey();
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllBytes(KeyPath, ProtectedData.Protect(key, KeyEntropy, DataProtectionScope.CurrentUser));
        return key;
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>The relay service. BOOST_API points it elsewhere, such as the stand-in in stubs/.</summary>
    public static string Api { get; set; } = Environment.GetEnvironmentVariable("BOOST_API") ?? "https://api.boostrelay.example";
    static readonly byte[] KeyEntropy = "ObvoLia.boost.key.v1"u8.ToArray();

    static readonly string[] BoosterApps = ["ExitLag", "wtfast", "NoPing", "mudfish", "GearUP", "LagoFast", "Haste", "Outfox"];
    // Their background parts do not count as running.
    static readonly string[] BackgroundParts = ["service", "svc", "update", "helper", "crash", "pm"];
    static readonly (string Adapter, string Product)[] Vpns =
    [
        ("CloudflareWARP", "Cloudflare WARP"), ("Cloudflare WARP", "Cloudflare WARP"),
        ("NordLynx", "NordVPN"), ("NordVPN", "NordVPN"),
        ("ProtonVPN", "Proton VPN"), ("Proton VPN", "Proton VPN"),
        ("Surfshark", "Surfshark"), ("ExpressVPN", "ExpressVPN"), ("Mullvad", "Mullvad"),
        ("Windscribe", "Windscribe"), ("Private Internet Access", "Private Internet Access"),
        ("TAP-Windows", "An OpenVPN tunnel"), ("OpenVPN", "An OpenVPN tunnel"), ("WireGuard", "A WireGuard tunnel"),
    ];
    public sealed record GameInfo(string Game, int Pid, DateTime StartedUtc);

    public static GameInfo? FindGame()
    {
        foreach (var p in Process.GetProcessesByName(RealEngineAdapter.FortniteProcess))
            using (p)
            {
                string? path = null;
                DateTime started = DateTime.UtcNow;
                try { path = p.MainModule?.FileName; started = p.StartTime.ToUniversalTime(); } catch { }
                var aleaRunning = CynovelDetect.AleaExes.Any(a => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(a)).Length > 0);
                // Alea's game runs from its own folder, so the program name alone is enough for it.
                // Only Epic's own copies qualify: a stray fortnite-shaped exe elsewhere is not the game.
                var game = aleaRunning || (path != null && !CynovelDetect.IsEpicInstall(path, CynovelDetect.EpicFortniteDirs()))
                    ? "cynovel" : "fortnite";
                return new GameInfo(game, p.Id, started);
            }
        return null;
    }

    /// <summary>Why Boost can't start for this game right now, or null when it can.</summary>
    public static Blocker? WhyNot(GameInfo? g)
    {
        // Either game works; the same message appears for whichever one it was looking for.
        if (g is null) return new Blocker("Open Cynovel or Fortnite first",
            "Boost tests the route to the game you are playing, so the game has to be running. Open it, wait for the lobby, then press Try again.");
        var names = Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch { return ""; } finally { p.Dispose(); } }).Where(n => n.Length > 0).ToList();
        var ifaces = NetworkInterface.GetAllNetworkInterfaces().Select(n => (n.Name, n.Description, Up: n.OperationalStatus == OperationalStatus.Up)).ToList();
        if (Conflict(names, ifaces) is { } blk) return blk;
        if (g.Game == "fortnite" && InFortniteMatch(g.StartedUtc)) return new Blocker("You're in a match",
            "Switching routes mid-match would disconnect you. Turn Boost on in the lobby between matches.");
        return null;
    }

    public static Blocker? Conflict(IEnumerable<string> processNames, IEnumerable<(string Name, string Description, bool Up)> adapters)
    {
        foreach (var n in processNames)
            foreach (var app in BoosterApps)
                if (n.StartsWith(app, StringComparison.OrdinalIgnoreCase)
                    && !BackgroundParts.Any(b => n[app.Length..].Contains(b, StringComparison.OrdinalIgnoreCase)))
                    return new Blocker($"{app} is running",
                        $"Two routing tools at once make both slower. Close {app} completely (right-click its icon by the clock and choose Exit), then press Try again.");
        foreach (var a in adapters.Where(a => a.Up && !a.Name.StartsWith("ObvoLia Boost", StringComparison.OrdinalIgnoreCase)))
        {
            var v = Vpns.FirstOrDefault(v => (a.Name + " " + a.Description).Contains(v.Adapter, StringComparison.OrdinalIgnoreCase));
            if (v.Product != null)
                return new Blocker($"{v.Product} is connected",
                    $"{v.Product} already sends your traffic through its own servers, so Boost can't route the game. Disconnect it (you can leave it installed), then press Try again.");
        }
        return null;
    }

    public static bool OnWifi()
    {
        try
        {
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && !n.Name.StartsWith("ObvoLia Boost", StringComparison.OrdinalIgnoreCase)
                    && n.GetIPProperties().GatewayAddresses.Any(gw => gw.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !gw.Address.Equals(IPAddress.Any)))
                .Select(n => n.NetworkInterfaceType).ToList();
            return up.Contains(NetworkInterfaceType.Wireless80211)
                && !up.Any(t => t is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet);
        }
        catch { return false; }
    }

    public static bool InFortniteMatch(DateTime gameStartedUtc)
    {
        try
        {
            var log = Path.Combine(ServerFinder.FortniteLogDir, "FortniteGame.log");
            if (!File.Exists(log)) return false;
            var m = FortniteLog.Parse(ServerFinder.ReadShared(log)).Matches.LastOrDefault();
            return m is not null && m.End is null && m.Start.UtcDateTime >= gameStartedUtc.AddMinutes(-1);
        }
        catch { return false; }
    }

    static BoostPipeClient? _client;

    /// <summary>Every status line the helper sends. The settings page uses it to update while open, and Boost
    /// keeps it so reopening that page shows what is running instead of the instructions.</summary>
    public static event Action<BoostStatus>? StatusChanged;
    public static event Action<BoostStatus>? SessionEnded;
    public static BoostStatus? Current { get; private set; }

    public static bool Active => Current is { Phase: not ("done" or "idle") };

    // The helper's log, on disk, so a problem someone reports can be read back here.
    public static string LogPath => Path.Combine(Root, "boost", "boost.log");
    public static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 200_000)
                File.WriteAllLines(LogPath, File.ReadAllLines(LogPath).TakeLast(500));
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}\n");
        }
        catch { }
    }

    public static async Task<Blocker?> StartAsync(BoostStatus? anyway = null)
    {
        if (BoostHost.Running() && Current is { Phase: not "done" }) return null;
        var g = FindGame();
        Log($"start v{typeof(BoostService).Assembly.GetName().Version?.ToString(3)}"
            + $" · game {(g is null ? "none" : $"{g.Game} pid {g.Pid}")}" + (anyway is null ? "" : " · anyway"));
        if (WhyNot(g) is { } blocker) return blocker;

        var list = g!.Game == "cynovel" ? "cynovel" : "nae";
        var priv = PrivateKey();
        var region = BoostRegions.Get((await PickRegionAsync(g.Game)).Pool);
        var start = new BoostStart
        {
            SessionId = Guid.NewGuid().ToString("N"), Game = g.Game, List = list, GamePid = g.Pid,
            PrivateKey = X25519.ToBase64(priv),
            Region = region.Pool,
            // Cynovel's game servers live there; for Fortnite what matters is that the pool's hosts probe fast.
            Targets = g.Game == "cynovel" ? region.CynovelTargets
                : await BoostTargets.FortniteBeaconAsync(region, region.MainPlace),
            TargetLabel = g.Game == "cynovel" ? region.CynovelLabel : region.FortniteLabel,
            AppVersion = typeof(BoostService).Assembly.GetName().Version?.ToString(3) ?? "",
            AppPath = Environment.ProcessPath ?? "",
            // A target the app saw alive works on its own, even if it is not in our cloud ranges.
            Force = anyway?.Target is not null,
            ForceTarget = anyway?.Target,
            // What it last measured, so an instant retry can pass it on.
            PriorDirect = anyway?.DirectSamples,
            PriorBoosted = anyway?.BoostedSamples,
            // And which relay it was reaching through, so the retry goes back through the same one.
            ForceRelay = BestRelay(anyway),
            Wifi = OnWifi(),
        };
        if (start.Targets.Length == 0) return new Blocker($"Can't reach {start.TargetLabel}",
            "Boost measures your ping to it. Check your connection, then press Try again.");

        // A dev file short-circuits the relay, for testing a build that is not released yet.
        if (File.Exists(DevPeerPath)) ApplyDevPeer(start, DevPeerPath);
        else if (await RegisterAsync(start, X25519.ToBase64(X25519.PublicKey(priv)), list) is { } refused) return refused;

        return await LaunchAsync(start);
    }

    /// <summary>
    /// Free route test: no game, no Pro. The helper measures each route and reports what it did.
    /// </summary>
    public static async Task<Blocker?> TestAsync()
    {
        if (BoostHost.Running() && Current is { Phase: not "done" }) return null;
        Log("route test v" + typeof(BoostService).Assembly.GetName().Version?.ToString(3));
        var procs = Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch { return ""; } finally { p.Dispose(); } }).Where(n => n.Length > 0).ToList();
        var adapters = NetworkInterface.GetAllNetworkInterfaces().Select(n => (n.Name, n.Description, Up: n.OperationalStatus == OperationalStatus.Up)).ToList();
        if (Conflict(procs, adapters) is { } blocked) return blocked;
        if (Account.Session is not { } session) return new Blocker("Sign in to test your routes",
            "The route test is free. Sign in with Discord from the top right, then press Test my routes again.");

        var priv = PrivateKey();
        // The pool hosts the relays, so it decides where Cynovel's test targets are too.
        var region = BoostRegions.Get((await PickRegionAsync("fortnite")).Pool);
        var start = new BoostStart
        {
            SessionId = Guid.NewGuid().ToString("N"), Game = "routetest", List = "nae", GamePid = 0,
            PrivateKey = X25519.ToBase64(priv), Region = region.Pool,
            Targets = region.CynovelTargets, TargetLabel = "Cynovel and Fortnite " + region.Name + " servers",
            TestOnly = true, AppVersion = typeof(BoostService).Assembly.GetName().Version?.ToString(3) ?? "",
            AppPath = Environment.ProcessPath ?? "", Wifi = OnWifi(),
        };
        try
        {
            var r = await Http.PostAsJsonAsync(Api + "/boost/test",
                new { session, device = Account.DeviceId, public_key = X25519.ToBase64(X25519.PublicKey(priv)), region = region.Pool, wifi = true });
            var j = await r.Content.ReadFromJsonAsync<JsonElement>();
            if (!r.IsSuccessStatusCode)
            {
                var err = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("error", out var e) ? e.GetString() : null;
                return err switch
                {
                    "test_limit" => new Blocker("That's today's route tests",
                        "You get 6 a day. Try again tomorrow, or get Pro and Boost tests your routes every time you turn it on."),
                    "boost_on" => new Blocker("Boost is on",
                        "Turn Boost off first: it is already using the routes it tested."),
                    "signed_out" => new Blocker("Sign in again",
                        "Your session ended. Sign in with Discord from the top right, then press Test my routes again."),
                    "beta_closed" => new Blocker("Net Boost is in closed testing", "It opens to more players soon."),
                    "unknown_relay" => NotInRegion(region),
                    _ => new Blocker("The route test isn't available right now", "Try again in a minute."),
                };
            }
            ReadRelays(start, j);
            var lists = j.GetProperty("groups").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.EnumerateArray().Select(x => x.GetString()!).ToArray());
            var fortnite = GroupsFor("fortnite", await BoostTargets.FortniteBeaconAsync(region, region.MainPlace), lists,
                await SecondTargetsAsync(region), region.Pool);
            start.Groups = CynovelGroups(lists.TryGetValue("cynovel", out var rt) ? rt : [], region.CynovelTargets, region.CynovelLabel)
                .Concat(fortnite.Where(g => g.Name != "aws" || g.Targets.Length > 0)).ToList();
            start.Allowed = start.Groups.SelectMany(g => g.Prefixes).Distinct().ToArray();
            start.Address = j.GetProperty("ip").GetString()!;
            start.Endpoint = j.GetProperty("endpoint").GetString()!;
            start.RelayPublicKey = j.GetProperty("relay_public_key").GetString()!;
            start.Api = Api; start.Session = session; start.Device = Account.DeviceId;
        }
        catch { return new Blocker("Can't reach the ObvoLia server", "Check your connection, then press Test my routes again."); }
        return await LaunchAsync(start);
    }

    /// <summary>Read the relay list from a register or test response into the start message.</summary>
    static void ReadRelays(BoostStart start, JsonElement j) => start.Relays =
        j.GetProperty("relays").EnumerateArray().Select(x => new RelayInfo
        {
            Name = Str(x, "name"), Cloud = Str(x, "cloud"), Endpoint = Str(x, "endpoint"),
            PublicKey = Str(x, "public_key"), Inner = Str(x, "inner") is { Length: > 0 } i ? i : "10.66.66.1",
            Label = Str(x, "label"), Where = Str(x, "where"),
        }).ToList();

    /// <summary>Start the helper, hand over the start message and wait for it to report back.</summary>
    static async Task<Blocker?> LaunchAsync(BoostStart start)
    {
        if (!BoostHost.Running())
            try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--boost-helper") { UseShellExecute = false, CreateNoWindow = true }); }
            catch (Exception e) { return new Blocker("Boost didn't start", $"Windows would not start the Boost helper: {e.Message}"); }
        if (!await ConnectAsync(10000)) return new Blocker("Boost didn't start",
            "Press Try again. If it keeps happening, post in #support with the file C:\\ProgramData\\ObvoLia\\boost\\boost.log.");
        _client!.Send(new PipeMessage { Cmd = "start", Start = start });
        return null;
    }

    public static void Stop()
    {
        if (_client is null && BoostHost.Running()) _ = ConnectAsync(3000).ContinueWith(_ => _client?.Send(new PipeMessage { Cmd = "stop" }));
        else _client?.Send(new PipeMessage { Cmd = "stop" });
    }

    /// <summary>
    /// Reconnect to a Boost started before this launch, and show what it has done so far. Without this
    /// the page says "Boost is off" while the adapter is still up, and the next click fails because the
    /// helper has the tunnel. Never starts the helper: there is nothing to attach to if it is not running.
    /// </summary>
    public static async Task AttachAsync()
    {
        if (BoostHost.Running()) await ConnectAsync(3000);
    }

    /// <summary>
    /// Subscribe before the helper is guaranteed to exist, so the first status line is not lost and the
    /// page can open already knowing what is running. Returns true when connected.
    /// </summary>
    static async Task<bool> ConnectAsync(int timeoutMs)
    {
        _client?.Dispose();
        var client = _client = new BoostPipeClient();
        _client.Message += (m) =>
        {
            if (m.Status is not null) { Current = m.Status; StatusChanged?.Invoke(m.Status); }
            // The helper went away mid-session (this client's pipe closed, not a replaced one's): nothing
            // is running any more, so the page returns to off.
            if (m.Cmd == "disconnected" && client == _client && Current is { Phase: not ("done" or "idle") } left)
            {
                Log("helper disconnected");
                left.Phase = "done"; left.Verdict = "off"; left.Message = "The Boost helper stopped, so Boost is off.";
                StatusChanged?.Invoke(left);
            }
            if (m.Cmd == "bye" && m.Status is not null)
            {
                Log($"session ended · {m.Status.Verdict} · {m.Status.Message}");
                SessionEnded?.Invoke(m.Status);
            }
        };
        return await _client.ConnectAsync(timeoutMs);
    }

    static async Task<Blocker?> RegisterAsync(BoostStart start, string publicKey, string list)
    {
        if (Account.Session is not { } session) return new Blocker("Sign in to use Boost",
            "Boost is part of Pro. Sign in with Discord from the top right, then press Try again.");
        try
        {
            var r = await Http.PostAsJsonAsync(Api + "/boost/peer",
                new { session, device = Account.DeviceId, public_key = publicKey, region = start.Region, list, wifi = true, ipv6 = true });
            var j = await r.Content.ReadFromJsonAsync<JsonElement>();
            if (!r.IsSuccessStatusCode)
            {
                var err = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("error", out var e) ? e.GetString() : null;
                return err switch
                {
                    "not_pro" => new Blocker("Boost is part of Pro", "Get Pro from the menu at the top right to use Net Boost."),
                    "beta_closed" => new Blocker("Net Boost is in closed testing", "It opens to more players soon."),
                    "device_limit" => new Blocker("This PC isn't one of your two Pro PCs", "Sign out on another PC first, or wait for an unused one to free up (30 days)."),
                    "signed_out" => new Blocker("Sign in again", "Your session ended. Sign in with Discord from the top right, then press Try again."),
                    "relay_full" or "relay_busy" => new Blocker("The Boost relay is full", "Too many players are on it right now. Try again in a few minutes."),
                    "unknown_relay" => NotInRegion(BoostRegions.Get(start.Region)),
                    _ => new Blocker("Boost isn't available right now", "Try again in a minute."),
                };
            }
            start.Address = j.GetProperty("ip").GetString()!;
            start.Endpoint = j.GetProperty("endpoint").GetString()!;
            start.RelayPublicKey = j.GetProperty("relay_public_key").GetString()!;
            // The home relay plus the rest of its pool, each with its own public hostname. Hosts are never
            // re-resolved here.
            if (j.TryGetProperty("relays", out var rs) && rs.ValueKind == JsonValueKind.Array
                && j.TryGetProperty("groups", out var gs) && gs.ValueKind == JsonValueKind.Object)
            {
                start.Relays = rs.EnumerateArray().Select(x => new RelayInfo
                {
                    Name = Str(x, "name"), Cloud = Str(x, "cloud"), Endpoint = Str(x, "endpoint"),
                    PublicKey = Str(x, "public_key"),
                    Inner = Str(x, "inner") is { Length: > 0 } inner ? inner : "10.66.66.1",
                    Label = Str(x, "label"), Where = Str(x, "where"),
                }).ToList();
                var lists = gs.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.EnumerateArray().Select(x => x.GetString()!).ToArray());
                var region = BoostRegions.Get(start.Region);
                start.Groups = GroupsFor(start.Game, start.Targets, lists,
                    start.Game == "fortnite" ? await SecondTargetsAsync(region) : null, region.Pool);
                start.Allowed = start.Groups.SelectMany(g => g.Prefixes).Distinct().ToArray();
            }
            else
                start.Allowed = j.GetProperty("allowed").EnumerateArray().Select(x => x.GetString()!).ToArray();
            start.RenewSeconds = j.TryGetProperty("renew_seconds", out var rn) ? rn.GetInt32() : 120;
            start.Api = Api; start.Session = session; start.Device = Account.DeviceId;
            return null;
        }
        catch { return new Blocker("Can't reach the ObvoLia server", "Check your connection, then press Try again."); }
    }

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// The clouds to compare for the game, in the order to list them.
    /// </summary>
    public static List<RouteGroup> GroupsFor(string game, string[] targets, IReadOnlyDictionary<string, string[]> lists,
        string[]? secondTargets = null, string? pool = null)
    {
        string[] L(string k) => lists.TryGetValue(k, out var v) ? v : [];
        var r = BoostRegions.Get(pool);
        if (game == "cynovel") return CynovelGroups(L("cynovel"), targets, r.CynovelLabel);
        var (azure, gcp) = r.Pool switch { "nac" => ("Texas", "Dallas"), "naw" => ("West", "Oregon"), _ => ("Virginia", "Virginia") };
        var list = new List<RouteGroup> { new()
        {
            Name = "aws", Label = "Epic's AWS " + r.MainPlace + " servers",
            Prefixes = L("aws"), Targets = targets,
        } };
        if (L("azure").Length > 0) list.Add(new() { Name = "azure", Label = $"Azure {azure} servers", Prefixes = L("azure") });
        if (L("gcp").Length > 0) list.Add(new() { Name = "gcp", Label = $"Google Cloud {gcp} servers", Prefixes = L("gcp") });
        if (r.SecondPlace is not null && L(r.SecondGroup).Length > 0 && secondTargets is { Length: > 0 })
        {
            list.Add(new() { Name = r.SecondGroup, Label = "Epic's AWS " + r.SecondPlace + " servers", Prefixes = L(r.SecondGroup), Targets = secondTargets });
            if (L("gcp-ohio").Length > 0) list.Add(new() { Name = "gcp-ohio", Label = "Google Cloud Ohio servers", Prefixes = L("gcp-ohio"), Follows = "aws-ohio" });
        }
        if (L("gcp-la").Length > 0) list.Add(new()
        {
            Name = "gcp-la", Label = "Google Cloud Los Angeles servers",
            Prefixes = L("gcp-la"), Follows = "aws",
        });
        return list;
    }

    /// <summary>
    /// The other AWS place worth measuring for this pool, if it has one.
    /// </summary>
    static async Task<string[]?> SecondTargetsAsync(BoostRegion r) =>
        r.SecondPlace is null ? null : await BoostTargets.FortniteBeaconAsync(r, r.SecondPlace);

    /// <summary>Said when the pick is one the relays this region actually host cannot serve: never a silent substitute.</summary>
    static Blocker NotInRegion(BoostRegion r) => new($"Boost isn't in {r.Name} yet",
        "Its relays there are not open yet. Pick another region on this page, or try again later.");

    /// <summary>What the page last showed, so its row can be redrawn once a past server's region is known.</summary>
    public static BoostRegions.Pick? LastRegion { get; private set; }

    /// <summary>Fires after <see cref="PickRegionAsync"/> settles, whichever path decided it.</summary>
    public static event Action<BoostRegions.Pick>? RegionPicked;

    /// <summary>
    /// The pool to use before the game exists: the saved choice when it is one, else where its past
    /// servers were hosted, else probed from here.
    /// </summary>
    public static async Task<BoostRegions.Pick> PickRegionAsync(string game)
    {
        string? saved = null;
        try { saved = AppSettings.Load().BoostRegion; } catch { }
        // A known saved pool decides on its own, so the logs are not read then.
        string? last = BoostRegions.Known(saved) || game == "cynovel" ? null : LastMatchPool();
        var ping = new System.Collections.Concurrent.ConcurrentDictionary<string, double?>();
        if (!BoostRegions.Known(saved) && last is null)
            await Task.WhenAll(BoostRegions.All.Select(async r => ping[r.Pool] = await LowestPingAsync(
                game == "cynovel" ? r.CynovelTargets : await BoostTargets.FortniteBeaconAsync(r, r.MainPlace))));
        var p = BoostRegions.Choose(saved, last, ping);
        Log($"region {p.Pool} · {p.Why}{(p.Ms is { } ms ? $" {ms:0} ms" : "")}{(ping.IsEmpty ? "" : " · " + string.Join(", ", ping.OrderBy(p => p.Key).Select(p => p.Key + " " + (p.Value is { } m ? $"{m:0}" : "--"))))}");
        LastRegion = p;
        RegionPicked?.Invoke(p);
        return p;
    }

    /// <summary>Which pool the newest Fortnite match was hosted in, per the regions feed. Null when unknown.</summary>
    public static string? LastMatchPool()
    {
        try
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-14);
            var last = ServerFinder.FortniteLogs()
                .SelectMany(f => { try { return FortniteLog.Parse(ServerFinder.ReadShared(f)).Matches; } catch { return (IEnumerable<MatchServer>)[]; } })
                .Where(x => x.Start >= cutoff).MaxBy(x => x.Start);
            return last is null ? null : BoostRegions.PoolOf(CloudRanges.Shared.Lookup(last.Ip));
        }
        catch { return null; }
    }

    /// <summary>Lowest ping to any of the hosts, or null when none of them answered.</summary>
    static async Task<double?> LowestPingAsync(string[] hosts)
    {
        var ms = await Task.WhenAll(hosts.Take(2).Select(async h =>
        {
            using var p = new Ping();
            double? best = null;
            for (int i = 0; i < 3; i++)
            {
                try { var reply = await p.SendPingAsync(h, 800); if (reply.Status == IPStatus.Success) best = Math.Min(best ?? double.MaxValue, reply.RoundtripTime); }
                catch { }
            }
            return best;
        }));
        return ms.Min();
    }

    public static List<RouteGroup> CynovelGroups(string[] prefixes, string[] targets, string label = "Cynovel's servers")
    {
        var groups = prefixes.Select(p => (p, Range: Prefix.Parse(p))).Select(x => new RouteGroup
        {
            Name = "cynovel-" + string.Join('-', x.Range.Address.ToString().Split('.').Take(3)),
            Label = "Cynovel server " + string.Join('.', x.Range.Address.ToString().Split('.').Take(3)) + ".x",
            Prefixes = [x.p],
            Targets = targets.Where(t => IPAddress.TryParse(t, out var a) && x.Range.Contains(a)).ToArray(),
        }).ToList();
        // The group holding the first target that any group holds goes first.
        var home = targets.Select(t => groups.FindIndex(g => g.Targets.Contains(t))).FirstOrDefault(i => i >= 0);
        if (home > 0) { var g = groups[home]; groups.RemoveAt(home); groups.Insert(0, g); }
        return groups is [{ Targets.Length: > 0 }, ..] ? groups
            : [new RouteGroup { Name = "cynovel", Label = label, Prefixes = prefixes, Targets = targets }];
    }

    /// <summary>The relay that gave the first route's group its lowest ping last time, so an instant retry
    /// goes back through it.</summary>
    public static string? BestRelay(BoostStatus? last) =>
        last?.Routes is { Count: > 0 } routes
            ? routes.Where(r => r.Group == routes[0].Group && r.Relay != "direct" && r.Ms is not null)
                .MinBy(r => r.Ms)?.Relay
            : null;

    static void ApplyDevPeer(BoostStart s, string path)
    {
        var f = File.ReadAllLines(path).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
        if (f.TryGetValue("PrivateKeyFile", out var pf) && File.Exists(pf)) s.PrivateKey = File.ReadAllText(pf).Trim();
        s.Address = f["Address"]; s.RelayPublicKey = f["RelayPublicKey"];
        s.Endpoint = f["Endpoint"];
        s.Allowed = f["AllowedIPs"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static SessionRecord? PendingSurvey() =>
        SessionStore.Load().LastOrDefault(r => r.NeedsSurvey);

    /// <summary>Fires when the stored sessions change, so an open page can redraw instead of polling.</summary>
    public static event Action? SessionsChanged;

    public static async Task SubmitSurveyAsync(SessionRecord r, string rating, string? note)
    {
        r.Rating = rating;
        r.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        SessionStore.Update(r);
        SessionsChanged?.Invoke();
        await UploadPendingAsync();
    }

    /// <summary>Upload each rated session once and mark it uploaded.</summary>
    public static async Task UploadPendingAsync()
    {
        if (Account.Session is not { } session) return;
        foreach (var r in SessionStore.Load().Where(r => !r.Uploaded && !r.NeedsSurvey))
        {
            try
            {
                // The record is its own JSON, so the app ships whatever fields it has without a schema change.
                var body = JsonSerializer.SerializeToElement(r, BoostJson.Default.SessionRecord);
                var resp = await Http.PostAsJsonAsync(Api + "/boost/session",
                    new { session, device = Account.DeviceId, body });
                if (resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
                { r.Uploaded = true; SessionStore.Update(r); }
            }
            catch { return; }   // offline: keep it and try next time
        }
    }
}
