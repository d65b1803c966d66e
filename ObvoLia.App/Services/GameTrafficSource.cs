using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using ObvoLia.NetBoost.Boost;

namespace ObvoLia.App.Services;

/// <summary>
/// The game's current match, read from that process's own UDP traffic (the kernel's network
/// events). A match is a steady two-way UDP flow with one public server: the busiest such flow in
/// the last full window is the match; with none the game is between matches. Needs an elevated
/// process, like DpcProbe; the constructor throws otherwise.
/// </summary>
public sealed class GameTrafficSource : IMatchSource
{
    private const string SessionName = "ObvoLia-GameTraffic";
    // A match carries tens of packets a second each way; lobby, DNS and NTP chatter stay far below
    // 50 per 5 s.
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);
    private const int MinPackets = 50;
    // DNS, NTP, SSDP, STUN and mDNS are never the match, however busy.
    private static readonly int[] ServicePorts = [53, 123, 1900, 3478, 3479, 5353];

    private readonly int _pid;
    private readonly object _gate = new();
    private readonly HashSet<IPAddress> _local;
    private readonly TraceEventSession _session;
    private Dictionary<(IPAddress Server, int Port), (int In, int Out)> _now = [], _last = [];
    private DateTime _windowStart = DateTime.UtcNow;

    public GameTrafficSource(int pid)
    {
        _pid = pid;
        _local = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).ToHashSet();
        // A session left by a crashed helper keeps its name; it is closed first, as DpcProbe does.
        try { TraceEventSession.GetActiveSession(SessionName)?.Dispose(); } catch { }
        _session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create) { StopOnDispose = true };
        _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        var kernel = _session.Source.Kernel;
        kernel.UdpIpSend += d => Count(d.ProcessID, d.saddr, d.sport, d.daddr, d.dport, outbound: true);
        kernel.UdpIpRecv += d => Count(d.ProcessID, d.saddr, d.sport, d.daddr, d.dport, outbound: false);
        kernel.UdpIpSendIPV6 += d => Count(d.ProcessID, d.saddr, d.sport, d.daddr, d.dport, outbound: true);
        kernel.UdpIpRecvIPV6 += d => Count(d.ProcessID, d.saddr, d.sport, d.daddr, d.dport, outbound: false);
        var src = _session.Source;
        // Process blocks until the session is disposed; the background thread just ends then.
        new Thread(() => { try { src.Process(); } catch { } }) { IsBackground = true, Name = "game-traffic" }.Start();
    }

    /// <summary>The match server's address and port, or null between matches.</summary>
    public (string Ip, int Port)? Current
    {
        get
        {
            lock (_gate)
            {
                Roll(DateTime.UtcNow);
                var best = _last.Where(f => f.Value.In >= MinPackets && f.Value.Out >= MinPackets)
                    .OrderByDescending(f => f.Value.In + f.Value.Out).Select(f => f.Key).FirstOrDefault();
                return best.Server == null ? null : (best.Server.ToString(), best.Port);
            }
        }
    }

    private void Count(int pid, IPAddress saddr, int sport, IPAddress daddr, int dport, bool outbound)
    {
        if (pid != _pid) return;
        // Which end is ours is told by the machine's own addresses, whichever way the event
        // names them.
        (IPAddress server, int port) = _local.Contains(daddr) && !_local.Contains(saddr) ? (saddr, sport) : (daddr, dport);
        if (server.IsIPv4MappedToIPv6) server = server.MapToIPv4();
        if (!Public(server) || ServicePorts.Contains(port)) return;
        lock (_gate)
        {
            Roll(DateTime.UtcNow);
            _now.TryGetValue((server, port), out var c);
            _now[(server, port)] = outbound ? (c.In, c.Out + 1) : (c.In + 1, c.Out);
        }
    }

    /// <summary>Closes the running window once it is full; a gap of two windows leaves nothing behind.</summary>
    private void Roll(DateTime now)
    {
        if (now - _windowStart < Window) return;
        _last = now - _windowStart >= Window * 2 ? [] : _now;
        _now = [];
        _windowStart = now;
    }

    private static bool Public(IPAddress a)
    {
        if (IPAddress.IsLoopback(a) || a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast || a.IsIPv6UniqueLocal) return false;
        if (a.AddressFamily != AddressFamily.InterNetwork) return true;
        byte[] b = a.GetAddressBytes();
        // Private, CGNAT, link-local, multicast and broadcast ranges are never a match server.
        return !(b[0] is 0 or 10 or >= 224 || (b[0] == 172 && b[1] is >= 16 and < 32) || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] is >= 64 and < 128));
    }

    public void Dispose()
    {
        try { _session.Dispose(); } catch { }
    }
}
