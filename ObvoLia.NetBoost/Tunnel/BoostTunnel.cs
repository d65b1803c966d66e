using System.ComponentModel;
using System.Diagnostics;

namespace ObvoLia.NetBoost.Tunnel;

/// <summary>
/// The WireGuard tunnel itself: adapter up, address, routes.
///
/// Routes go in through IP Helper as on-link routes (next hop 0.0.0.0), keyed by the adapter's LUID.
/// </summary>
public sealed class BoostTunnel : IDisposable
{
    public const string AdapterName = "ObvoLia Boost";
    private const string TunnelType = "ObvoLia";
    // Stable adapter GUID.
    private static readonly Guid AdapterGuid = new("5c7a1f0e-4b3d-4d8e-9a51-2b7e3c9f6d10");

    private nint _handle;

    public string Name { get; private set; } = AdapterName;
    public ulong Luid { get; private set; }
    public TunnelConfig Config { get; private set; } = null!;

    private HashSet<Prefix> _routes = [];

    private BoostTunnel(TunnelConfig config) => Config = config;

    /// <summary>Create, configure, and bring the tunnel up; routes the game over it.</summary>
    /// <param name="config">Address, MTU, peers and routes of the tunnel</param>
    /// <remarks>On any failure the adapter is closed again, so a failed connect never leaves an orphan nic behind.</remarks>
    public static BoostTunnel Up(TunnelConfig config)
    {
        // Peers are normalized before anything is built, so the stored Config matches what the
        // driver gets.
        config = config with { Peers = Normalize(config.Peers) };
        var t = new BoostTunnel(config);
        var step = "load the WireGuard driver";
        try
        {
            WireGuardNative.EnsureLoaded();

            step = "create the Boost adapter";
            (t._handle, t.Name) = CreateAdapter();
            t.Luid = WireGuardNative.Luid(t._handle);

            step = "configure the tunnel";
            WireGuardNative.SetConfig(t._handle, WireGuardConfig.Build(config));

            step = "give the adapter its address";
            IpHelper.AddAddress(t.Luid, config.Address);
            step = "bring the adapter up";
            WireGuardNative.SetUp(t._handle, true);
            // MTU comes after the adapter is up. Its failure is ignored and does not fail Up.
            SetMtu(t.Name, config.Mtu);
            step = "add the game routes";
            var routes = config.AllowedIps;
            IpHelper.AddRoutes(t.Luid, routes);
            t._routes = [.. routes];
            return t;
        }
        catch (Exception ex)
        {
            // Dispose brings the adapter down and closes it. The exception names the last step
            // that began.
            t.Dispose();
            throw new BoostTunnelException(step, ex);
        }
    }

    /// <summary>
    /// Add/remove/repoint relays without restarting the tunnel. Relays no longer listed are removed, and the routes follow the new set.
    /// </summary>
    /// <exception cref="BoostTunnelException">The driver refused a route or the config</exception>
    public void Apply(IReadOnlyList<PeerConfig> peers)
    {
        if (_handle == 0) throw new ObjectDisposedException(nameof(BoostTunnel));
        var step = "change the Boost relays";
        try
        {
            var norm = Normalize(peers);
            // Peers are matched by public key. Any current peer whose key is missing from the new
            // list is sent to the driver for removal.
            var remove = Config.Peers
                .Where(o => !norm.Any(n => n.PublicKey.AsSpan().SequenceEqual(o.PublicKey)))
                .Select(o => o.PublicKey).ToList();
            var desired = norm.SelectMany(p => p.AllowedIps).ToHashSet();

            step = "remove old game routes";
            // Stale routes go first, then the driver config, then the new routes. The deleted
            // routes leave _routes at once; if a later step throws, the rest of _routes and Config
            // keep their old values.
            var stale = _routes.Except(desired).ToList();
            IpHelper.DeleteRoutes(Luid, stale);
            _routes.ExceptWith(stale);
            step = "configure the tunnel";
            WireGuardNative.SetConfig(_handle, WireGuardConfig.BuildUpdate(norm, remove));
            step = "add the game routes";
            IpHelper.AddRoutes(Luid, desired.Except(_routes).ToList());
            // Only prefixes that actually changed are deleted or added, so routes that stay never
            // drop out.
            _routes = desired;
            Config = Config with { Peers = norm };
        }
        catch (Exception ex)
        {
            throw new BoostTunnelException(step, ex);
        }
    }

    /// <summary>Subtract every endpoint server from every peer's route set; a prefix goes to the first peer that has it</summary>
    /// <remarks>Otherwise the relays' own traffic would be routed into the tunnel</remarks>
    public static List<PeerConfig> Normalize(IReadOnlyList<PeerConfig> peers)
    {
        var endpoints = peers.Select(p => p.Endpoint.Address).ToList();
        var taken = new HashSet<Prefix>();
        // `taken.Add` returns false for a prefix already given to an earlier peer, so an identical
        // prefix stays only with the first peer that lists it.
        return peers.Select(p => p with
        {
            AllowedIps = PrefixMath.Exclude(p.AllowedIps, endpoints).Where(taken.Add).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Create the adapter. If the name is taken, close the stale adapter and try again; failing that, use "ObvoLia Boost {pid}" with a fresh GUID.
    /// </summary>
    private static (nint Handle, string Name) CreateAdapter()
    {
        try { return (WireGuardNative.Create(AdapterName, TunnelType, AdapterGuid), AdapterName); }
        catch (Win32Exception)
        {
            // Any error while closing the stale adapter is swallowed; the second Create decides
            // what happens next.
            try { var stale = WireGuardNative.Open(AdapterName); if (stale != 0) WireGuardNative.Close(stale); }
            catch { }
            try { return (WireGuardNative.Create(AdapterName, TunnelType, AdapterGuid), AdapterName); }
            catch (Win32Exception)
            {
                // The process id keeps the fallback name apart from the taken one, and a fresh
                // GUID avoids clashing with the fixed one.
                var name = $"{AdapterName} {Environment.ProcessId}";
                return (WireGuardNative.Create(name, TunnelType, Guid.NewGuid()), name);
            }
        }
    }

    public List<WireGuardConfig.PeerState> PeerStates()
    {
        // After Dispose this returns an empty list rather than calling the driver.
        if (_handle == 0) return [];
        var size = WireGuardNative.ConfigSize(Config.Peers.Count, Config.Peers.Sum(p => p.AllowedIps.Count));
        return WireGuardConfig.ReadPeers(WireGuardNative.GetConfig(_handle, size));
    }

    public WireGuardConfig.PeerStats? Stats() => WireGuardConfig.Total(PeerStates());

    public WireGuardConfig.PeerStats? Stats(byte[] publicKey) =>
        PeerStates().FirstOrDefault(p => p.PublicKey.AsSpan().SequenceEqual(publicKey))?.Stats;

    /// <summary>Set the adapter's MTU through netsh; a failure is ignored.</summary>
    private static void SetMtu(string adapter, int mtu)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh",
                $"interface ipv4 set subinterface \"{adapter}\" mtu={mtu} store=active")
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true });
            // Waits at most five seconds; if netsh hasn't exited by then, it is not stopped.
            p?.WaitForExit(5000);
        }
        catch { }
    }

    public void Dispose()
    {
        // The handle is cleared before use, so a second Dispose returns at once.
        var h = _handle; _handle = 0;
        if (h == 0) return;
        // A failed state change must not stop Close.
        try { WireGuardNative.SetUp(h, false); } catch { }
        WireGuardNative.Close(h);
    }
}

/// <summary>A tunnel step that failed, with where it gave up.</summary>
public sealed partial class BoostTunnelException : Exception
{
    /// <summary>What was being done ("bring the adapter up")</summary>
    public string Step { get; }

    public BoostTunnelException(string step, Exception inner) : base($"{step}: {inner.Message}", inner) => Step = step;

    /// <summary>The Win32 error, when the step was a call into wireguard.dll or iphlpapi.dll</summary>
    public int? Code => InnerException is Win32Exception w ? w.NativeErrorCode : null;

    /// <summary>Status-line wording, not <see cref="Exception.Message"/></summary>
    public string Short => $"{Step} · {Code?.ToString() ?? InnerException!.GetType().Name} · {InnerException!.Message}";
}
