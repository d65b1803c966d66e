using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ObvoLia.NetBoost.Boost;

/// <summary>What one measurement of a route's latency knows how to do — ICMP ping, or a 16-byte packet to a UDP echo (51821).</summary>
public abstract class Probe : IDisposable
{
    public abstract Task<double?> SendAsync(int timeoutMs = 900);
    public abstract void Dispose();
    public const int EchoPort = 51821;
    public static Probe For(string address, bool udp) => udp ? new UdpEcho(IPAddress.Parse(address)) : new Icmp(IPAddress.Parse(address));

    private sealed class Icmp(IPAddress ip) : Probe
    {
        private readonly Ping _ping = new();
        public override async Task<double?> SendAsync(int timeoutMs = 900)
        {
            try { var r = await _ping.SendPingAsync(ip, timeoutMs); return r.Status == IPStatus.Success ? r.RoundtripTime : null; }
            catch { return null; }
        }
        public override void Dispose() => _ping.Dispose();
    }

    public sealed class UdpEcho : Probe
    {
        /// <summary>
        /// Control code for SIO_UDP_CONNRESET; the zeroed four-byte input turns the flag off.
        /// </summary>
        private const int SioUdpConnReset = -1744830452;
        private readonly IPEndPoint _ep;
        private readonly UdpClient _udp = new(AddressFamily.InterNetwork);
        private uint _seq;
        /// <summary>Windows can raise an ICMP error as a fake SocketException on a reused UDP socket, so switch off the ConnectionReset flag that causes it.</summary>
        public UdpEcho(IPAddress ip, int port = EchoPort)
        {
            _ep = new(ip, port);
            // Failures are swallowed; without this, the socket may still throw on ICMP errors.
            try { if (OperatingSystem.IsWindows()) _udp.Client.IOControl(SioUdpConnReset, new byte[4], null); } catch { }
        }
        public static byte[] Packet(uint seq)
        {
            // Layout: 4-byte tag, 4-byte big-endian sequence, 8 random bytes so each packet can be
            // told apart from older replies.
            var b = new byte[16];
            "NBP1"u8.CopyTo(b);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), seq);
            RandomNumberGenerator.Fill(b.AsSpan(8));
            return b;
        }
        public override async Task<double?> SendAsync(int timeoutMs = 900)
        {
            var sent = Packet(++_seq);
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                // The clock starts before the send, so the time covers the send, the wait, and
                // skipping stale replies.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await _udp.SendAsync(sent, _ep, cts.Token);
                UdpReceiveResult r;
                // A late reply to an earlier, timed-out probe won't match and is dropped; the time
                // limit covers the whole loop.
                do { r = await _udp.ReceiveAsync(cts.Token); } while (!r.Buffer.AsSpan().SequenceEqual(sent));   // someone else on this socket may still have an answer queued
                return Math.Round(sw.Elapsed.TotalMilliseconds, 1);
            }
            catch { return null; }
        }
        public override void Dispose() => _udp.Dispose();
    }
}
